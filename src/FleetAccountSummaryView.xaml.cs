/*
 * Turns button clicks on a fleet account screen into calls on the bound
 * FleetAccountSummaryWorkflow and on static controller methods that take the hosting MainWindow.
 * Filter changes update the workflow first. Only when the workflow reports backend paging do they
 * then reload invoices with refresh: true, while Load More fetches with refresh: false. Payment
 * buttons pass their choice through the window's selectedFleetOrder and selectedFleetPaymentOrders
 * fields, which are set before ShowFleetAccountPayment is called. Two overlays, delete
 * confirmation and advanced filter, are opened and closed here, and Escape closes one of them,
 * checking the delete overlay first.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelreVo;

public partial class FleetAccountSummaryView : UserControl
{
    public FleetAccountSummaryView()
    {
        InitializeComponent();
    }
    /// <summary>
    /// Looked up on every read. It is null when the control is not hosted in a MainWindow, and each
    /// handler that needs it then returns without doing anything.
    /// </summary>
    private MainWindow? WindowHost => Window.GetWindow(this) as MainWindow;

    private async void Filter_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is FleetAccountSummaryWorkflow workflow &&
            sender is Button button && button.Tag is string filter)
        {
            workflow.SetFilter(filter);
            // Without backend paging no reload is made, so SetFilter is the whole action.
            if (workflow.RequiresBackendPaging &&
                WindowHost is { } filterWindow)
            {
                await CustomerFleetController.LoadFleetInvoicePageAsync(filterWindow, refresh: true);
            }
        }
    }
    private void PostPayment_Click(object sender, RoutedEventArgs e)
    {
        if (WindowHost is not { } window) return;
        // Both selection fields are reset so the payment screen opens without a single order or an
        // order set left from an earlier action.
        window.selectedFleetOrder = null;
        window.selectedFleetPaymentOrders = Array.Empty<OrderSummary>();
        CustomerFleetController.ShowFleetAccountPayment(window);
    }
    private void MarkSelectedPaid_Click(object sender, RoutedEventArgs e)
    {
        if (WindowHost is not { } window ||
            DataContext is not FleetAccountSummaryWorkflow workflow)
        {
            return;
        }
        var selected = workflow.SelectedInvoices();
        // With no invoices selected the click does nothing and shows no message.
        if (selected.Count == 0) return;
        // The single order is cleared so the selected invoice list is the only selection passed to
        // the payment screen.
        window.selectedFleetOrder = null;
        window.selectedFleetPaymentOrders = selected;
        CustomerFleetController.ShowFleetAccountPayment(window);
    }

    private async void EditProfile_Click(object sender, RoutedEventArgs e)
    {
        if (WindowHost is { } window)
        {
            await OneScreenCustomerFleetController.OpenFleetAccountProfileEditAsync(window);
        }
    }

    private void Vehicles_Click(object sender, RoutedEventArgs e)
    {
        if (WindowHost is not { } window) return;
        CustomerFleetController.ShowFleetVehicles(window);
    }

    private void Activity_Click(object sender, RoutedEventArgs e)
    {
        if (WindowHost is not { } window) return;
        CustomerFleetController.ShowFleetActivity(window);
    }

    private void DeleteAccount_Click(object sender, RoutedEventArgs e)
    {
        // The overlay opens only when an account is selected and the workflow allows deletion;
        // otherwise the click is ignored.
        if (WindowHost is not { } window ||
            window.selectedFleetAccount is not { } account ||
            DataContext is not FleetAccountSummaryWorkflow workflow ||
            !workflow.CanDeleteAccount)
        {
            return;
        }

        DeleteAccountNameText.Text = account.Name;
        DeleteConfirmationErrorText.Text = "";
        DeleteAccountOverlay.Visibility = Visibility.Visible;
        ConfirmDeleteAccountButton.Focus();
    }

    private void DeleteAccountCancel_Click(object sender, RoutedEventArgs e) =>
        CloseDeleteConfirmation();

    private async void DeleteAccountConfirm_Click(object sender, RoutedEventArgs e)
    {
        if (WindowHost is not { } window) return;
        DeleteConfirmationErrorText.Text = "";
        // Disabled while the delete call is awaited so the confirm button can't start a second
        // delete, and re-enabled in finally whether the call succeeds, fails or throws.
        ConfirmDeleteAccountButton.IsEnabled = false;
        try
        {
            if (await CustomerFleetController.DeleteSelectedFleetAccountAsync(window))
            {
                CloseDeleteConfirmation();
                return;
            }
            // On failure the window's FooterRight text is shown if it has content, else a fixed
            // message; for example a blank FooterRight gives the fixed message.
            DeleteConfirmationErrorText.Text = string.IsNullOrWhiteSpace(window.FooterRight)
                ? "The fleet account was not deleted. Refresh it and try again."
                : window.FooterRight;
        }
        finally
        {
            ConfirmDeleteAccountButton.IsEnabled = true;
        }
    }

    private void AdvancedFilter_Click(object sender, RoutedEventArgs e)
    {
        // The filter overlay opens only once the workflow has authoritative detail.
        if (DataContext is not FleetAccountSummaryWorkflow workflow ||
            !workflow.HasAuthoritativeDetail)
        {
            return;
        }
        // Fields are filled from the current criteria so reopening the overlay shows the active
        // filter.
        var criteria = workflow.AdvancedFilter;
        FilterFromDate.SelectedDate = criteria.DateFrom;
        FilterToDate.SelectedDate = criteria.DateTo;
        FilterYearText.Text = criteria.Year;
        FilterMakeText.Text = criteria.Make;
        FilterModelText.Text = criteria.Model;
        FilterPlateVinText.Text = criteria.PlateOrVin;
        FilterErrorText.Text = "";
        AdvancedFilterOverlay.Visibility = Visibility.Visible;
        FilterFromDate.Focus();
    }

    private void AdvancedFilterCancel_Click(object sender, RoutedEventArgs e) =>
        CloseAdvancedFilter();

    private async void AdvancedFilterClear_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is FleetAccountSummaryWorkflow workflow)
        {
            // The filter is cleared before the overlay closes and before any reload, so the reload
            // uses the cleared criteria.
            workflow.ClearAdvancedFilter();
            CloseAdvancedFilter();
            if (workflow.RequiresBackendPaging &&
                WindowHost is { } clearWindow)
            {
                await CustomerFleetController.LoadFleetInvoicePageAsync(clearWindow, refresh: true);
            }
        }
        else CloseAdvancedFilter();
    }

    private async void AdvancedFilterApply_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not FleetAccountSummaryWorkflow workflow) return;
        // Non-blank picker text with no SelectedDate means the text did not parse as a date, for
        // example "31/02". Blank text just leaves that bound open.
        if ((!string.IsNullOrWhiteSpace(FilterFromDate.Text) && !FilterFromDate.SelectedDate.HasValue) ||
            (!string.IsNullOrWhiteSpace(FilterToDate.Text) && !FilterToDate.SelectedDate.HasValue))
        {
            FilterErrorText.Text = "Enter valid From and To dates.";
            return;
        }
        // The workflow checks the remaining fields. On failure its error text is shown and the
        // overlay stays open with the entered values.
        if (!workflow.TryApplyAdvancedFilter(
                FilterFromDate.SelectedDate,
                FilterToDate.SelectedDate,
                FilterYearText.Text,
                FilterMakeText.Text,
                FilterModelText.Text,
                FilterPlateVinText.Text,
                out var error))
        {
            FilterErrorText.Text = error;
            return;
        }
        // The overlay closes before the awaited reload, so it is already hidden while the page
        // loads.
        CloseAdvancedFilter();
        if (workflow.RequiresBackendPaging &&
            WindowHost is { } applyWindow)
        {
            await CustomerFleetController.LoadFleetInvoicePageAsync(applyWindow, refresh: true);
        }
    }

    private async void LoadMore_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is FleetAccountSummaryWorkflow workflow &&
            workflow.RequiresBackendPaging &&
            WindowHost is { } window)
        {
            // refresh: false asks for the next page instead of restarting from the first.
            await CustomerFleetController.LoadFleetInvoicePageAsync(window, refresh: false);
        }
    }

    private void View_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // If both overlays were visible, one Escape closes only the delete confirmation. Other
        // keys pass through untouched.
        if (DeleteAccountOverlay.Visibility == Visibility.Visible)
        {
            CloseDeleteConfirmation();
            e.Handled = true;
        }
        else if (AdvancedFilterOverlay.Visibility == Visibility.Visible)
        {
            CloseAdvancedFilter();
            e.Handled = true;
        }
    }

    private void CloseAdvancedFilter()
    {
        // Clearing the error here keeps a stale message from reappearing when the overlay is
        // opened again.
        AdvancedFilterOverlay.Visibility = Visibility.Collapsed;
        FilterErrorText.Text = "";
    }

    private void CloseDeleteConfirmation()
    {
        DeleteAccountOverlay.Visibility = Visibility.Collapsed;
        DeleteConfirmationErrorText.Text = "";
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Reloads the whole account detail for the selected account; with no account selected
        // nothing happens.
        if (WindowHost is { } window && window.selectedFleetAccount is { } account)
        {
            await CustomerFleetController.ShowFleetAccountDetailAsync(window, account);
        }
    }

    private void OrderRow_Click(object sender, RoutedEventArgs e)
    {
        if (WindowHost is not { } window) return;
        // Row buttons take their DataContext from the ledger row they sit in, which supplies the
        // order.
        if (sender is Button button && button.DataContext is FleetAccountLedgerRow row)
        {
            CustomerFleetController.ShowFleetOrderActions(window, row.Order);
        }
    }

    private void OrderAction_Click(object sender, RoutedEventArgs e)
    {
        if (WindowHost is not { } window ||
            sender is not Button button ||
            button.DataContext is not FleetAccountLedgerRow row)
        {
            return;
        }
        if (!row.IsOutstanding)
        {
            // Paid rows open the order actions instead of taking a payment.
            CustomerFleetController.ShowFleetOrderActions(window, row.Order);
            return;
        }
        window.selectedFleetOrder = row.Order;
        window.selectedFleetPaymentOrders = Array.Empty<OrderSummary>();
        // The amount is prefilled with the full balance in two-decimal form in the current
        // culture, so a balance of 125.5 becomes "125.50", or "125,50" where the culture uses a
        // decimal comma.
        window.FleetPaymentScreen.AmountText = row.Order.BalanceDue.ToString(
            "0.00",
            CultureInfo.CurrentCulture);
        CustomerFleetController.ShowFleetAccountPayment(window);
    }

    private void EmailInvoice_Click(object sender, RoutedEventArgs e)
    {
        if (WindowHost is not { } window ||
            sender is not Button button ||
            button.DataContext is not FleetAccountLedgerRow row)
        {
            return;
        }
        // Missing account, profile or email all fall back to an empty address, and the overlay
        // still opens.
        PaidOrderFollowUpController.PrepareReceiptEmailForOrder(
            window,
            row.Order.Id,
            window.selectedFleetAccount?.Profile?.Email ?? "");
        PaidOrderFollowUpController.ShowReceiptEmailOverlay(window);
    }
}
