/*
 * Exposes the main window's bindable view state as computed properties. These properties gate
 * invoice and order actions, turn shell flags into WPF Visibility values, and back the preview
 * workspace's vehicle, customer, services, invoice and payment overlays. Most getters read private
 * fields or call Host-side controllers, so they recompute on every read and depend on change
 * notifications raised elsewhere to refresh bindings. The order-context predicates build on each
 * other: persisted order, then one-screen draft, then the edit and action gates. Setters go
 * through Set; where a value feeds other displays, a true result from Set triggers an extra
 * notification or a controller refresh so captions and totals follow.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace MelreVo
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Only a non-null, non-zero id counts as a persisted order, so an id of 0 behaves like
        /// having no order.
        /// </summary>
        internal bool HasPersistedOrderContext() => activeOrderId is not null and not 0;
        /// <summary>
        /// A draft requires a null id, so with an id of 0 neither this nor HasPersistedOrderContext
        /// is true, and no order context exists at all.
        /// </summary>
        internal bool IsOneScreenDraftOrderActive() => oneScreenOrderEnabled && oneScreenDraftOrderActive && !activeOrderClosed && activeOrderId is null;
        internal bool HasActiveOrderOrOneScreenDraft() => HasPersistedOrderContext() || IsOneScreenDraftOrderActive();
        internal bool CanEditOneScreenOrderContext() => oneScreenOrderEnabled && !activeOrderClosed && HasActiveOrderOrOneScreenDraft();
        /// <summary>
        /// Payment and save share the same three conditions, and the quote action delegates to
        /// save, so all three switch on and off together.
        /// </summary>
        internal bool CanUseInvoicePaymentAction() => HasActiveOrderOrOneScreenDraft() && InvoiceLines.Count > 0 && CanEditActiveInvoice();
        internal bool CanSaveActiveQuoteOrInvoice() => HasActiveOrderOrOneScreenDraft() && InvoiceLines.Count > 0 && CanEditActiveInvoice();
        internal bool CanUseInvoiceQuoteAction() => CanSaveActiveQuoteOrInvoice();
        /// <summary>
        /// The clear button replaces the primary action only when the setting is on and the active
        /// order is not a quote; quotes keep the normal action.
        /// </summary>
        internal bool UseClearInvoicePrimaryAction() => settings.UseClearInvoiceButton && !activeOrderIsQuote;
        /// <summary>
        /// Unlike payment, a discount needs a persisted order, so it stays unavailable on a
        /// one-screen draft until an id exists.
        /// </summary>
        internal bool CanUseInvoiceDiscountAction() => HasPersistedOrderContext() && CanEditActiveInvoice() && InvoiceLines.Count > 0;
        /// <summary>
        /// Removal checks for a positive discount rather than for invoice lines, so it stays
        /// available even after every line is removed.
        /// </summary>
        internal bool CanRemoveInvoiceDiscountAction() => HasPersistedOrderContext() && CanEditActiveInvoice() && orderDiscountAmount > 0m;
        /// <summary>
        /// The mutable invoice buttons show for a persisted order or a draft, as long as the
        /// invoice can still be edited.
        /// </summary>
        public Visibility InvoiceMutableActionsVisibility => HasActiveOrderOrOneScreenDraft() && CanEditActiveInvoice() ? Visibility.Visible : Visibility.Collapsed;
        public Visibility QuotePrintActionVisibility => IsQuoteEditingScreen() ? Visibility.Visible : Visibility.Collapsed;
        public bool InvoiceLinesEditable => CanEditActiveInvoice();

        public Visibility BackVisibility => CanNavigateBack() ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Home and Start New use the same rule: hidden before authentication, on the login and
        /// splash screens, and throughout first setup.
        /// </summary>
        public Visibility HomeVisibility =>
            api.IsAuthenticated && currentScreen is not ("login" or "splash") && !AuthenticationController.IsFirstSetupScreen(Host)
                ? Visibility.Visible
                : Visibility.Collapsed;
        public string SyncButtonText => "Sync";
        public bool IsManualSyncing => isManualSyncing;
        public Visibility StartNewVisibility =>
            api.IsAuthenticated && currentScreen is not ("login" or "splash") && !AuthenticationController.IsFirstSetupScreen(Host)
                ? Visibility.Visible
                : Visibility.Collapsed;
        /// <summary>
        /// Unlike Home, the support phone stays visible during first setup once the user is
        /// authenticated.
        /// </summary>
        public Visibility SupportPhoneVisibility =>
            api.IsAuthenticated && currentScreen is not ("login" or "splash")
                ? Visibility.Visible
                : Visibility.Collapsed;
        /// <summary>
        /// Falls back to a generic label when no number is configured or it is only whitespace.
        /// </summary>
        public string SupportPhoneDisplay =>
            string.IsNullOrWhiteSpace(supportPhone) ? "Support" : supportPhone;
        /// <summary>
        /// Dials the support number through the operating system's tel: handler, falling back to
        /// showing the number in the footer.
        /// </summary>
        internal void OpenSupportPhone()
        {
            // Keeps only digits and '+', so "(555) 010-1234" becomes "5550101234" and the URI
            // carries no spaces or punctuation.
            var digits = new string((supportPhone ?? string.Empty)
                .Where(character => char.IsDigit(character) || character == '+')
                .ToArray());
            // A null or digit-free number does nothing: no dial attempt, no footer message.
            if (digits.Length == 0) return;

            try
            {
                // UseShellExecute hands the tel: URI to whatever handler Windows has registered;
                // if none is registered, Process.Start throws and the catch runs.
                Process.Start(new ProcessStartInfo($"tel:{digits}") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Shows the raw configured number, not the stripped digits, so the user can dial
                // it by hand.
                FooterRight = $"Call PitPro POS Support: {supportPhone}";
                FileLogger.Warning($"Could not open the Windows phone handler: {ex.Message}");
                // Refreshes the shell so the new footer text appears.
                ShellPresentationController.RefreshShell(Host, true);
            }
        }
        /// <summary>
        /// Back is hidden on root-like screens. In one-screen mode the services screen acts as the
        /// root. During first setup, only the printer picker allows going back.
        /// </summary>
        internal bool CanNavigateBack() =>
            currentScreen is not ("open" or "login" or "device-registration" or "payment-complete" or "main-menu") &&
            !(oneScreenOrderEnabled && currentScreen == "services") &&
            (!AuthenticationController.IsFirstSetupScreen(Host) || AuthenticationController.IsFirstSetupPrinterPicker(Host));

        /// <summary>
        /// True only for an open, persisted one-screen order with a positive id that is sitting on
        /// a legacy guided screen. A service-products page inside a custom service category with
        /// more than one navigation level returns false.
        /// </summary>
        internal bool ShouldReturnOneScreenBackToServices() =>
            oneScreenOrderEnabled &&
            activeOrderId is > 0 &&
            !activeOrderClosed &&
            !(currentScreen == "service-products" && productPageCustomServiceCategory && customServiceNavigation.Count > 1) &&
            IsOneScreenLegacyGuidedScreen(currentScreen);

        /// <summary>
        /// Membership is an exact, case-sensitive match against the listed screen names.
        /// </summary>
        internal static bool IsOneScreenLegacyGuidedScreen(string screen) =>
            screen is "quick-odometer" or "vehicle-lookup" or "quick-quarts" or "customer-add" or "oil-products" or
                "vehicle-vin-required" or "manual-vehicle-model" or "vehicle-confirm" or "customer-search" or "customer-detail" or
                "customer-review" or "filter-products" or "vehicle-odometer" or "customer-confirm" or "service-products" or
                "manual-vehicle-make" or "manual-vehicle-year" or "manual-vehicle-engine" or "complete-vehicle-profile" or
                "complete-vehicle-profile-vin" or "new-vehicle" or "oil-choices" or "oil-viscosity";
        public Visibility SetupNavigationVisibility =>
            AuthenticationController.IsFirstSetupScreen(Host) ? Visibility.Collapsed : Visibility.Visible;
        public Visibility StartNewOverlayVisibility => showStartNewOverlay ? Visibility.Visible : Visibility.Collapsed;
        public Visibility OpenOrderActionOverlayVisibility =>
            showOpenOrderActionOverlay ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Shows a placeholder title when no open-order action is pending.
        /// </summary>
        public string OpenOrderActionOrderNumber =>
            pendingOpenOrderAction?.OrderNumber ?? "Open Order";
        /// <summary>
        /// Joins the vehicle identity (built from plate, VIN and the quick-sale flag), the vehicle
        /// and the customer into one line through CompactJoin.
        /// </summary>
        public string OpenOrderActionIdentity
        {
            get
            {
                if (pendingOpenOrderAction is null) return "Select what you want to do with this order.";
                return ProductNavigationPolicy.CompactJoin(
                    VehicleIdentityPolicy.OrderVehicleIdentity(
                        pendingOpenOrderAction.Plate,
                        pendingOpenOrderAction.Vin,
                        pendingOpenOrderAction.IsQuickSale),
                    pendingOpenOrderAction.Vehicle,
                    pendingOpenOrderAction.Customer);
            }
        }
        /// <summary>
        /// Empty when nothing is pending; otherwise the bay plus the total formatted as currency in
        /// the current culture.
        /// </summary>
        public string OpenOrderActionMeta => pendingOpenOrderAction is null
            ? ""
            : ProductNavigationPolicy.CompactJoin(
                pendingOpenOrderAction.Bay,
                pendingOpenOrderAction.Total.ToString("C"));
        public Visibility QuickSaleVehicleOverlayVisibility =>
            showQuickSaleVehicleOverlay ? Visibility.Visible : Visibility.Collapsed;
        public Visibility OneScreenManualVehicleVisibility =>
            selectingOneScreenVehicle && oneScreenOrderEnabled ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Width drops to 0 when hidden so the grid reclaims the column; when shown it takes one
        /// star share of the remaining space.
        /// </summary>
        public System.Windows.GridLength OneScreenManualVehicleColumnWidth =>
            selectingOneScreenVehicle && oneScreenOrderEnabled
                ? new System.Windows.GridLength(1, System.Windows.GridUnitType.Star)
                : new System.Windows.GridLength(0);
        public Visibility OneScreenCustomerOverlayVisibility =>
            showOneScreenCustomerOverlay ? Visibility.Visible : Visibility.Collapsed;
        public Visibility OneScreenCustomerVehicleOverlayVisibility =>
            showOneScreenCustomerVehicleOverlay ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The close button hides when a vehicle selection is required, which leaves picking a
        /// vehicle as the only way out.
        /// </summary>
        public Visibility OneScreenCustomerVehicleCloseVisibility =>
            oneScreenCustomerVehicleSelectionRequired ? Visibility.Collapsed : Visibility.Visible;
        public Visibility OneScreenStyleOverlayVisibility =>
            showOneScreenStyleOverlay ? Visibility.Visible : Visibility.Collapsed;
        public Visibility AutoDataOneScreenPreviewVisibility =>
            showAutoDataOneScreenPreview ? Visibility.Visible : Visibility.Collapsed;
        public Visibility AutoDataVehicleFinderOverlayVisibility =>
            showAutoDataVehicleFinderOverlay ? Visibility.Visible : Visibility.Collapsed;
        public Visibility AutoDataPreviewVehicleSearchVisibility =>
            autoDataPreviewVehicleManualMode ? Visibility.Collapsed : Visibility.Visible;
        public Visibility AutoDataPreviewVehicleManualVisibility =>
            autoDataPreviewVehicleManualMode ? Visibility.Visible : Visibility.Collapsed;
        public string AutoDataPreviewVehicleFinderTitle =>
            autoDataPreviewVehicleManualMode ? "Create vehicle" : "Vehicle finder";
        /// <summary>
        /// Manual mode gets creation instructions. Search mode names the preview customer when one
        /// is set; otherwise it falls back to a generic search prompt.
        /// </summary>
        public string AutoDataPreviewVehicleFinderSubtitle => autoDataPreviewVehicleManualMode
            ? "Enter a VIN or choose Year → Make → Model → Engine. This fills the selected preview bay."
            : string.IsNullOrWhiteSpace(AutoDataPreviewCustomerName)
                ? "Search saved vehicles by exact VIN or plate, or create a vehicle from the catalog."
                : $"Choose one of {AutoDataPreviewCustomerName}'s vehicles, search another VIN/plate, or create a new vehicle.";
        public Visibility AutoDataCustomerOverlayVisibility =>
            showAutoDataCustomerOverlay ? Visibility.Visible : Visibility.Collapsed;
        public Visibility AutoDataTechOverlayVisibility =>
            showAutoDataTechOverlay ? Visibility.Visible : Visibility.Collapsed;
        public Visibility AutoDataLineOverlayVisibility =>
            showAutoDataLineOverlay ? Visibility.Visible : Visibility.Collapsed;
        public Visibility AutoDataPaymentOverlayVisibility =>
            showAutoDataPaymentOverlay ? Visibility.Visible : Visibility.Collapsed;
        public Visibility AutoDataEnhancedServicesOverlayVisibility =>
            showAutoDataEnhancedServicesOverlay ? Visibility.Visible : Visibility.Collapsed;
        public Visibility AutoDataPreviewServicesComboVisibility =>
            autoDataPreviewEnhancedSelectionsEnabled ? Visibility.Collapsed : Visibility.Visible;
        public Visibility AutoDataPreviewEnhancedServicesButtonVisibility =>
            autoDataPreviewEnhancedSelectionsEnabled ? Visibility.Visible : Visibility.Collapsed;
        public string AutoDataPreviewEnhancedSelectionsText =>
            autoDataPreviewEnhancedSelectionsEnabled ? "Enhanced Selections on" : "Enhanced Selections off";
        public Brush AutoDataPreviewEnhancedSelectionsBackground =>
            autoDataPreviewEnhancedSelectionsEnabled ? MainWindow.AutoDataPreviewEnhancedOnBackground : MainWindow.AutoDataPreviewEnhancedOffBackground;
        public Brush AutoDataPreviewEnhancedSelectionsForeground =>
            autoDataPreviewEnhancedSelectionsEnabled ? MainWindow.AutoDataPreviewEnhancedOnForeground : MainWindow.AutoDataPreviewEnhancedOffForeground;
        /// <summary>
        /// Drops heading entries (case-insensitive match on Action) and builds a new array on every
        /// read.
        /// </summary>
        public IReadOnlyList<AutoDataPreviewServiceMenuOption> AutoDataPreviewEnhancedServiceItems =>
            AutoDataPreviewServiceMenuItems
                .Where(item => !string.Equals(item.Action, "heading", StringComparison.OrdinalIgnoreCase))
                .ToArray();
        /// <summary>
        /// Uses the label of the first heading entry as the title, or "Services" when there is
        /// none.
        /// </summary>
        public string AutoDataPreviewEnhancedServicesTitle =>
            AutoDataPreviewServiceMenuItems.FirstOrDefault(item => string.Equals(item.Action, "heading", StringComparison.OrdinalIgnoreCase))?.Label ?? "Services";
        /// <summary>
        /// Picks a prompt from the kinds of actions present, checked in priority order.
        /// </summary>
        public string AutoDataPreviewEnhancedServicesSubtitle
        {
            get
            {
                // Each check re-reads AutoDataPreviewEnhancedServiceItems, which rebuilds the
                // filtered array.
                if (AutoDataPreviewEnhancedServiceItems.Count == 0)
                    return "No selections are available yet. Use Back to Services or close this window.";
                // Viscosity wins over product choices, so a list holding both "viscosity|..." and
                // "product..." actions shows the viscosity prompt.
                if (AutoDataPreviewEnhancedServiceItems.Any(item => item.Action.StartsWith("viscosity|", StringComparison.OrdinalIgnoreCase)))
                    return "Choose the viscosity. Vehicle matches are highlighted in green.";
                // A "product" prefix does not match "oil-product" actions, so this branch decides
                // oil lists on its own.
                if (AutoDataPreviewEnhancedServiceItems.Any(item => item.Action.StartsWith("oil-product", StringComparison.OrdinalIgnoreCase)))
                    return "Choose the oil product. Vehicle matches are marked before you add the line.";
                if (AutoDataPreviewEnhancedServiceItems.Any(item => item.Action.StartsWith("product", StringComparison.OrdinalIgnoreCase)))
                    return "Choose the product or service item to add. Vehicle matches are marked when available.";
                return "Tap an icon to keep moving through the same service, oil, filter, and product choices.";
            }
        }
        public bool AutoDataPreviewVehicleSearchInProgress => autoDataPreviewVehicleSearchInProgress;
        public Visibility AutoDataPreviewVehicleSearchSpinnerVisibility =>
            autoDataPreviewVehicleSearchInProgress ? Visibility.Visible : Visibility.Collapsed;
        public string AutoDataPreviewVehicleSearchText
        {
            get => autoDataPreviewVehicleSearchText;
            // Search text is stored uppercased through OrderInputPolicy.Uppercase, so VIN and
            // plate input stays in one case.
            set => Set(ref autoDataPreviewVehicleSearchText, OrderInputPolicy.Uppercase(value));
        }
        public string AutoDataPreviewVehicleSearchMessage
        {
            get => autoDataPreviewVehicleSearchMessage;
            set => Set(ref autoDataPreviewVehicleSearchMessage, value);
        }
        public VehicleSummary? AutoDataPreviewVehicleSelection
        {
            get => autoDataPreviewVehicleSelection;
            set => Set(ref autoDataPreviewVehicleSelection, value);
        }
        public bool AutoDataPreviewCustomerSearchInProgress => autoDataPreviewCustomerSearchInProgress;
        public Visibility AutoDataPreviewCustomerSearchSpinnerVisibility =>
            autoDataPreviewCustomerSearchInProgress ? Visibility.Visible : Visibility.Collapsed;
        public string AutoDataPreviewCustomerSearchText
        {
            get => autoDataPreviewCustomerSearchText;
            set => Set(ref autoDataPreviewCustomerSearchText, value);
        }
        public string AutoDataPreviewCustomerSearchMessage
        {
            get => autoDataPreviewCustomerSearchMessage;
            set => Set(ref autoDataPreviewCustomerSearchMessage, value);
        }
        public CustomerSummary? AutoDataPreviewCustomerSelection
        {
            get => autoDataPreviewCustomerSelection;
            set => Set(ref autoDataPreviewCustomerSelection, value);
        }
        /// <summary>
        /// Only a case-insensitive "search" selects the search step; any other value, including an
        /// empty string, shows the edit step.
        /// </summary>
        public bool AutoDataPreviewCustomerIsSearchStep =>
            string.Equals(autoDataPreviewCustomerOverlayStep, "search", StringComparison.OrdinalIgnoreCase);
        public Visibility AutoDataPreviewCustomerSearchStepVisibility =>
            AutoDataPreviewCustomerIsSearchStep ? Visibility.Visible : Visibility.Collapsed;
        public Visibility AutoDataPreviewCustomerEditStepVisibility =>
            AutoDataPreviewCustomerIsSearchStep ? Visibility.Collapsed : Visibility.Visible;
        public string AutoDataPreviewCustomerOverlayTitle =>
            AutoDataPreviewCustomerIsSearchStep ? "Find customer" : "Review customer";
        public string AutoDataPreviewCustomerOverlaySubtitle =>
            AutoDataPreviewCustomerIsSearchStep
                ? "Search and choose a customer, or start a new customer record for this preview bay."
                : "Update the customer details here, then confirm to place this customer on the main screen.";
        /// <summary>
        /// An empty or whitespace draft name is labelled as a new customer.
        /// </summary>
        public string AutoDataPreviewCustomerEditCaption =>
            string.IsNullOrWhiteSpace(AutoDataPreviewCustomerDraftName) ? "NEW CUSTOMER DETAILS" : "CUSTOMER DETAILS";
        public string AutoDataPreviewCustomerDraftName
        {
            get => autoDataPreviewCustomerDraftName;
            set
            {
                // The caption depends on the draft name, so it is re-notified only when Set
                // reports a real change.
                if (Set(ref autoDataPreviewCustomerDraftName, value))
                    OnPropertyChanged(nameof(AutoDataPreviewCustomerEditCaption));
            }
        }
        public string AutoDataPreviewCustomerDraftAccountNumber
        {
            get => autoDataPreviewCustomerDraftAccountNumber;
            set => Set(ref autoDataPreviewCustomerDraftAccountNumber, value);
        }
        public string AutoDataPreviewCustomerDraftStreet
        {
            get => autoDataPreviewCustomerDraftStreet;
            set => Set(ref autoDataPreviewCustomerDraftStreet, value);
        }
        public string AutoDataPreviewCustomerDraftZip
        {
            get => autoDataPreviewCustomerDraftZip;
            set => Set(ref autoDataPreviewCustomerDraftZip, value);
        }
        public string AutoDataPreviewCustomerDraftPhone
        {
            get => autoDataPreviewCustomerDraftPhone;
            set => Set(ref autoDataPreviewCustomerDraftPhone, value);
        }
        /// <summary>
        /// Sums every line's price, taxable or not.
        /// </summary>
        internal decimal AutoDataPreviewInvoiceSubtotal => AutoDataPreviewInvoiceLines.Sum(line => line.Price);
        /// <summary>
        /// Includes only lines flagged Taxable.
        /// </summary>
        internal decimal AutoDataPreviewTaxableSubtotal => AutoDataPreviewInvoiceLines.Where(line => line.Taxable).Sum(line => line.Price);
        internal decimal AutoDataPreviewTaxAmount => Math.Round(AutoDataPreviewTaxableSubtotal * 0m, 2, MidpointRounding.AwayFromZero);
        internal decimal AutoDataPreviewPostTaxSubtotal => AutoDataPreviewInvoiceSubtotal + AutoDataPreviewTaxAmount;
        /// <summary>
        /// Post-tax subtotal minus discount and coupon, floored at zero. For example, 40.00 with a
        /// 15.00 discount and a 30.00 coupon gives 0.00, not -5.00.
        /// </summary>
        internal decimal AutoDataPreviewInvoiceTotalAmount => Math.Max(
            0m,
            AutoDataPreviewPostTaxSubtotal - Host.AutoDataPreviewDiscountAmount - Host.AutoDataPreviewCouponAmount);
        /// <summary>
        /// Tendered is parsed from the formatted entry text, so every tendered, remaining and
        /// change display follows that text.
        /// </summary>
        internal decimal AutoDataPreviewPaymentTenderedAmount =>
            AutoDataPreviewPolicy.ParseMoney(autoDataPreviewPaymentEntryText);
        /// <summary>
        /// The due amount reuses the invoice total text, so both always show the same value.
        /// </summary>
        public string AutoDataPreviewInvoiceTotalText =>
            AutoDataPreviewInvoiceTotalAmount.ToString("C", CultureInfo.CurrentCulture);
        public string AutoDataPreviewPaymentDueText => AutoDataPreviewInvoiceTotalText;
        public string AutoDataPreviewPaymentTenderedText =>
            AutoDataPreviewPaymentTenderedAmount.ToString("C", CultureInfo.CurrentCulture);
        /// <summary>
        /// Remaining and change are both clamped at zero, so at most one is non-zero. For example,
        /// a 50.00 total with 60.00 tendered gives 0.00 remaining and 10.00 change.
        /// </summary>
        public string AutoDataPreviewPaymentRemainingText => Math.Max(0m, AutoDataPreviewInvoiceTotalAmount - AutoDataPreviewPaymentTenderedAmount)
            .ToString("C", CultureInfo.CurrentCulture);
        public string AutoDataPreviewPaymentChangeText => Math.Max(0m, AutoDataPreviewPaymentTenderedAmount - AutoDataPreviewInvoiceTotalAmount)
            .ToString("C", CultureInfo.CurrentCulture);
        public string AutoDataPreviewPaymentMethodText => autoDataPreviewPaymentMethod;
        /// <summary>
        /// The action caption names the currently selected payment method.
        /// </summary>
        public string AutoDataPreviewPaymentActionText => $"Done - {autoDataPreviewPaymentMethod}";
        public string AutoDataPreviewPaymentStatusText => autoDataPreviewPaymentStatusText;
        public string AutoDataPreviewPaymentEntryText
        {
            get => autoDataPreviewPaymentEntryText;
            set
            {
                // Input is reformatted before it is stored. Payment totals refresh only when the
                // formatted text differs from the current value.
                if (Set(ref autoDataPreviewPaymentEntryText, AutoDataPreviewPolicy.FormatMoneyInput(value)))
                    AutoDataPreviewController.RefreshAutoDataPreviewPaymentTotals(Host);
            }
        }
        /// <summary>
        /// Each method button gets its background, foreground and border from the controller, keyed
        /// by a method name that must match the one stored as the selected method.
        /// </summary>
        public Brush AutoDataPreviewPaymentCashBackground =>
            AutoDataPreviewController.AutoDataPreviewPaymentMethodBackground(Host, "Cash");
        public Brush AutoDataPreviewPaymentCardBackground =>
            AutoDataPreviewController.AutoDataPreviewPaymentMethodBackground(Host, "Card");
        public Brush AutoDataPreviewPaymentFleetBackground =>
            AutoDataPreviewController.AutoDataPreviewPaymentMethodBackground(Host, "Fleet");
        public Brush AutoDataPreviewPaymentCheckBackground =>
            AutoDataPreviewController.AutoDataPreviewPaymentMethodBackground(Host, "Check");
        public Brush AutoDataPreviewPaymentCashForeground =>
            AutoDataPreviewController.AutoDataPreviewPaymentMethodForeground(Host, "Cash");
        public Brush AutoDataPreviewPaymentCardForeground =>
            AutoDataPreviewController.AutoDataPreviewPaymentMethodForeground(Host, "Card");
        public Brush AutoDataPreviewPaymentFleetForeground =>
            AutoDataPreviewController.AutoDataPreviewPaymentMethodForeground(Host, "Fleet");
        public Brush AutoDataPreviewPaymentCheckForeground =>
            AutoDataPreviewController.AutoDataPreviewPaymentMethodForeground(Host, "Check");
        public Brush AutoDataPreviewPaymentCashBorderBrush =>
            AutoDataPreviewController.AutoDataPreviewPaymentMethodBorderBrush(Host, "Cash");
        public Brush AutoDataPreviewPaymentCardBorderBrush =>
            AutoDataPreviewController.AutoDataPreviewPaymentMethodBorderBrush(Host, "Card");
        public Brush AutoDataPreviewPaymentFleetBorderBrush =>
            AutoDataPreviewController.AutoDataPreviewPaymentMethodBorderBrush(Host, "Fleet");
        public Brush AutoDataPreviewPaymentCheckBorderBrush =>
            AutoDataPreviewController.AutoDataPreviewPaymentMethodBorderBrush(Host, "Check");
        /// <summary>
        /// Row height steps with window height: 1080 gives 36, 1000 gives 30, and 800 gives 24.
        /// </summary>
        public double AutoDataPreviewInvoiceRowHeight
        {
            get
            {
                // Before layout ActualHeight is 0, so the declared Height is used; an unset Height
                // is NaN and yields the 24 default.
                var height = ActualHeight > 0 ? ActualHeight : Height;
                if (double.IsNaN(height) || height <= 0) return 24;
                if (height >= 1040) return 36;
                if (height >= 920) return 30;
                return 24;
            }
        }
        /// <summary>
        /// The header row is 2 units taller than a body row, so it tracks the same height steps.
        /// </summary>
        public GridLength AutoDataPreviewInvoiceHeaderHeight => new(AutoDataPreviewInvoiceRowHeight + 2);
        public GridLength AutoDataPreviewInvoiceBodyRowHeight => new(AutoDataPreviewInvoiceRowHeight);
        public bool AutoDataPreviewServicesDropDownOpen
        {
            get => autoDataPreviewServicesDropDownOpen;
            set => Set(ref autoDataPreviewServicesDropDownOpen, value);
        }
        public string AutoDataPreviewDiscountText
        {
            get => autoDataPreviewDiscountText;
            set
            {
                // Discount and coupon feed the invoice total, so a change refreshes the total
                // bindings rather than only the payment totals.
                if (Set(ref autoDataPreviewDiscountText, AutoDataPreviewPolicy.FormatMoneyInput(value)))
                    AutoDataPreviewController.RefreshAutoDataPreviewTotalBindings(Host);
            }
        }
        public string AutoDataPreviewCouponText
        {
            get => autoDataPreviewCouponText;
            set
            {
                // Uses the same formatting and refresh path as the discount field, since both
                // amounts are subtracted from the total.
                if (Set(ref autoDataPreviewCouponText, AutoDataPreviewPolicy.FormatMoneyInput(value)))
                    AutoDataPreviewController.RefreshAutoDataPreviewTotalBindings(Host);
            }
        }
        /// <summary>
        /// The dollar-mode button is highlighted only when the discount mode is exactly "$".
        /// </summary>
        public Brush AutoDataPreviewDiscountDollarBackground => MainWindow.AutoDataPreviewModeBackground(autoDataPreviewDiscountMode == "$");
    }
}
