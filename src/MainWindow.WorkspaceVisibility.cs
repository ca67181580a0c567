/*
 * Maps the window's current screen name and overlay flags to WPF Visibility values, and passes
 * discount and splash settings through to their screen objects.
 */
using WINDOWS = System.Windows;
using System.Windows;
using System.Printing;


namespace MelreVo
{
    public partial class MainWindow : WINDOWS.Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Setting the text first reconfigures the discount screen with the current invoice
        /// subtotal, tax amount and coupon mode, so the new target total is read against up-to-date
        /// order figures.
        /// </summary>
        public string DiscountTargetTotalText { get => DiscountScreen.TargetTotalText; set { DiscountScreen.Configure(PaymentEntryController.InvoiceSubtotal(Host), orderTaxAmount, orderDiscountCouponMode); DiscountScreen.TargetTotalText = value; } }

        /// <summary>
        /// Both the login and device-registration screens share this panel.
        /// </summary>
        public WINDOWS.Visibility LoginVisibility => currentScreen is "login" or "device-registration" ? WINDOWS.Visibility.Visible : WINDOWS.Visibility.Collapsed;
        public WINDOWS.Visibility FleetPaymentVisibility => showFleetPaymentOverlay ? WINDOWS.Visibility.Visible : WINDOWS.Visibility.Collapsed;
        public WINDOWS.Visibility ReprintWorkspaceVisibility => currentScreen is "reprint-search" or "reprint-detail" ? WINDOWS.Visibility.Visible : WINDOWS.Visibility.Collapsed;
        /// <summary>
        /// Five screen names share the tools workspace.
        /// </summary>
        public WINDOWS.Visibility ToolsWorkspaceVisibility => currentScreen is "tools" or "parts-lookup" or "obd2-lookup" or "obd2-scan" or "inspection" ? WINDOWS.Visibility.Visible : WINDOWS.Visibility.Collapsed;
        public WINDOWS.Visibility InvoiceFinderVisibility => currentScreen == "invoice-finder" ? WINDOWS.Visibility.Visible : WINDOWS.Visibility.Collapsed;
        /// <summary>
        /// Hidden while spec history is showing, even when the fitments card is active.
        /// </summary>
        public WINDOWS.Visibility SpecFitmentsVisibility => activeSpecCardId == "spec-fitments" && !showSpecHistory ? WINDOWS.Visibility.Visible : WINDOWS.Visibility.Collapsed;
        internal bool showSplash { get => ApplicationStatusScreen.SplashVisible; set => ApplicationStatusScreen.SplashVisible = value; }
    }
}
