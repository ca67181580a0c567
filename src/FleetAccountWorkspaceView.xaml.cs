/*
 * Code-behind that sends ledger button clicks to CustomerFleetController or
 * ReprintTransactionsController through the hosting MainWindow. Each handler returns silently when
 * the view is not inside a MainWindow, or when the sender or DataContext is not the expected row
 * or workflow. The payment paths set the window's selectedFleetOrder and
 * selectedFleetPaymentOrders before showing the payment screen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Globalization;

namespace MelreVo;

public partial class FleetAccountWorkspaceView : UserControl
{
    public FleetAccountWorkspaceView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Looked up on each access, so it is null until the control is placed in a MainWindow.
    /// </summary>
    private MainWindow? WindowHost => Window.GetWindow(this) as MainWindow;

    private void OrderRow_Click(object sender, RoutedEventArgs e)
    {
        if (WindowHost is not { } window) return;
        if (sender is Button { DataContext: FleetAccountLedgerRow row })
            CustomerFleetController.ShowFleetOrderActions(window, row.Order);
    }

    private void VehicleRow_Click(object sender, RoutedEventArgs e)
    {
        if (WindowHost is not { } window) return;
        if (sender is Button { DataContext: FleetVehicleLedgerRow row })
            CustomerFleetController.ShowFleetVehicleVisits(window, row.VehicleId);
    }

    private void OrderAction_Click(object sender, RoutedEventArgs e)
    {
        if (WindowHost is not { } window) return;
        if (sender is not Button { DataContext: FleetAccountLedgerRow row }) return;
        // Settled rows open the order actions; outstanding rows go straight to a payment prefilled
        // with their balance.
        if (!row.IsOutstanding)
        {
            CustomerFleetController.ShowFleetOrderActions(window, row.Order);
            return;
        }

        StartInvoicePayment(window, row.Order);
    }

    private void PostAccountPayment_Click(object sender, RoutedEventArgs e)
    {
        if (WindowHost is not { } window) return;
        // Clearing both selections opens the payment screen with no preselected invoice or invoice
        // set.
        window.selectedFleetOrder = null;
        window.selectedFleetPaymentOrders = [];
        CustomerFleetController.ShowFleetAccountPayment(window);
    }

    private async void ViewVisit_Click(object sender, RoutedEventArgs e)
    {
        if (WindowHost is not { } window) return;
        if (DataContext is not FleetAccountWorkspaceWorkflow { SelectedOrder: { } order }) return;
        // These flags are set before the reprint screen opens, so it returns to the fleet account
        // rather than to today's closed orders.
        window.reprintReturnToFleetAccount = true;
        window.reprintReturnToTodayClosedOrders = false;
        await ReprintTransactionsController.ShowReprintOrderAsync(window, order);
    }

    private void PayInvoice_Click(object sender, RoutedEventArgs e)
    {
        if (WindowHost is not { } window) return;
        if (DataContext is not FleetAccountWorkspaceWorkflow { SelectedOrder: { } order }) return;
        StartInvoicePayment(window, order);
    }

    private static void StartInvoicePayment(MainWindow window, OrderSummary order)
    {
        window.selectedFleetOrder = order;
        window.selectedFleetPaymentOrders = [];
        // Prefilled before the screen opens, using the current culture; for example, a balance of
        // 125.5 shows as "125.50".
        window.FleetPaymentScreen.AmountText = order.BalanceDue.ToString("0.00", CultureInfo.CurrentCulture);
        CustomerFleetController.ShowFleetAccountPayment(window);
    }
}
