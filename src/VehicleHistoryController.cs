/*
 * Builds the customer vehicle order-history screens as extension methods on MainWindow, keeping
 * all state in that window's fields. The list method checks the selected customer, resets or keeps
 * paging, then fetches one page of orders and turns it into cards with optional Previous/Next
 * slots. Opening a card calls the detail method, which needs the vehicle saved by the list method.
 * It loads the sale lines, totals and print identity, copies the detail's location, payment and
 * staff data into print-context fields, and shows a closed-order invoice view.
 * ClearVehicleOrderHistoryPrintContext empties those same fields.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MelreVo;

/// <summary>
/// Holds no state of its own; every value it reads or writes lives on the MainWindow passed as the
/// extension receiver.
/// </summary>
internal static class VehicleHistoryController
{
    /// <summary>
    /// Pass resetPage false to reload at the current page index and size, for example when moving
    /// between pages; true starts again at the first page.
    /// </summary>
    internal static async Task ShowCustomerVehicleOrderHistoryAsync(this MainWindow __mainWindow, VehicleSummary vehicle, bool resetPage = true)
    {
        var customer = __mainWindow.selectedCustomer;
        // With no saved customer (null or a non-positive Id), only the footer message changes and
        // the current screen stays as it was.
        if (customer is null || customer.Id <= 0)
        {
            __mainWindow.FooterRight = "Select the customer who owns this vehicle before opening history.";
            return;
        }

        // Copies the Id once so both fetches below filter by the same customer.
        var historyCustomerId = customer.Id;
        if (resetPage)
        {
            __mainWindow.vehicleOrderHistoryPageIndex = 0;
            __mainWindow.vehicleOrderHistoryPageSize = __mainWindow.VehicleOrderHistoryPageSize();
        }
        // Screen state is set before the load, so the title shows this vehicle even while orders
        // are loading. The detail method later reads customerVehicleHistoryVehicle.
        __mainWindow.customerVehicleHistoryVehicle = vehicle;
        __mainWindow.selectedVehicle = vehicle;
        __mainWindow.selectedReprintOrder = null;
        __mainWindow.selectedPrintIdentity = null;
        // Wipes the location, payment and staff values left from a previously opened sale before
        // this vehicle's list is shown.
        __mainWindow.ClearVehicleOrderHistoryPrintContext();
        __mainWindow.currentScreen = "customer-order-history";
        __mainWindow.HeaderTitle = "Order History";
        __mainWindow.ScreenTitle = vehicle.DisplayName;
        __mainWindow.ScreenSubtitle = "Completed sales for this vehicle. Open a card to review the saved sale details.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;

        await __mainWindow.WithBusyAsync("Loading order history", async () =>
        {
            // The API page is 1-based, so index 0 requests page 1.
            var orders = await __mainWindow.api.GetVehicleOrdersAsync(vehicle.Id, historyCustomerId, __mainWindow.vehicleOrderHistoryPageIndex + 1, __mainWindow.vehicleOrderHistoryPageSize, __mainWindow.lifetime.Token);
            // Moves back one page if a later page comes back empty. For example, index 2 asks for
            // page 3; if that is empty, the index becomes 1 and page 2 is fetched instead.
            if (orders.Count == 0 && __mainWindow.vehicleOrderHistoryPageIndex > 0)
            {
                __mainWindow.vehicleOrderHistoryPageIndex--;
                orders = await __mainWindow.api.GetVehicleOrdersAsync(vehicle.Id, historyCustomerId, __mainWindow.vehicleOrderHistoryPageIndex + 1, __mainWindow.vehicleOrderHistoryPageSize, __mainWindow.lifetime.Token);
            }
            // A next page is only assumed when the API returns more rows than the page size. Those
            // extra rows are not shown, because Take below keeps only the first pageSize orders.
            __mainWindow.vehicleOrderHistoryHasNext = orders.Count > __mainWindow.vehicleOrderHistoryPageSize;
            __mainWindow.Cards.Clear();
            foreach (var order in orders.Take(__mainWindow.vehicleOrderHistoryPageSize))
            {
                __mainWindow.Cards.Add(new ActionCard
                {
                    Id = "customer-order-history-entry",
                    Title = order.OrderNumber,
                    Subtitle = ProductNavigationPolicy.CompactJoin(order.Date, order.Odometer is null ? "Mileage not recorded" : $"Odometer {order.Odometer.Value:N0}"),
                    Meta = ProductNavigationPolicy.CompactJoin(order.Status, order.Total.ToString("C")),
                    Icon = "\uE8A5",
                    Accent = __mainWindow.green,
                    EmphasizeMeta = true,
                    IsOrderSummary = true,
                    PhotoCount = order.PhotoCount,
                    Payload = order
                });
            }

            // The placeholder card appears only when no order card was added.
            if (__mainWindow.Cards.Count == 0)
            {
                __mainWindow.Cards.Add(__mainWindow.InfoCard("customer-order-history-empty", "No completed orders", "This vehicle does not have a completed sale yet.", "History", __mainWindow.orange, "\uE81C"));
            }

            // The slots come only from PaginationSlots. A "previous" or "next" slot becomes the
            // matching menu card, and any other slot value becomes a spacer card.
            var showPrevious = __mainWindow.vehicleOrderHistoryPageIndex > 0;
            if (showPrevious || __mainWindow.vehicleOrderHistoryHasNext)
            {
                foreach (var slot in ResponsiveLayoutPolicy.PaginationSlots(__mainWindow.Cards.Count, __mainWindow.CardColumns, showPrevious, __mainWindow.vehicleOrderHistoryHasNext))
                {
                    __mainWindow.Cards.Add(slot switch
                    {
                        "previous" => __mainWindow.MenuCard("customer-order-history-prev", "Previous", $"Go to page {__mainWindow.vehicleOrderHistoryPageIndex}", "Order history", __mainWindow.blue, "\uE72B"),
                        "next" => __mainWindow.MenuCard("customer-order-history-next", "Next", $"Go to page {__mainWindow.vehicleOrderHistoryPageIndex + 2}", "Order history", __mainWindow.green, "\uE72A"),
                        _ => ProductNavigationPolicy.PaginationSpacerCard()
                    });
                }
            }
        });

        // Runs after the busy block has finished, whether or not any cards were added.
        __mainWindow.RefreshShell(true);
    }

    /// <summary>
    /// Must be reached from the history list, because it needs customerVehicleHistoryVehicle and a
    /// selected customer with a positive Id; otherwise it only sets a footer message.
    /// </summary>
    internal static async Task ShowCustomerVehicleOrderDetailAsync(this MainWindow __mainWindow, OrderSummary order)
    {
        if (__mainWindow.customerVehicleHistoryVehicle is null)
        {
            __mainWindow.FooterRight = "Select a customer vehicle first.";
            return;
        }
        var historyCustomer = __mainWindow.selectedCustomer;
        if (historyCustomer is null || historyCustomer.Id <= 0)
        {
            __mainWindow.FooterRight = "Select the customer who owns this vehicle before opening history.";
            return;
        }

        VehicleOrderDetailResult? detail = null;
        // Invoice lines and totals are replaced inside the busy block, right after the detail
        // arrives.
        await __mainWindow.WithBusyAsync("Loading sale details", async () =>
        {
            detail = await __mainWindow.api.GetVehicleOrderDetailAsync(__mainWindow.customerVehicleHistoryVehicle.Id, historyCustomer.Id, order.Id, __mainWindow.lifetime.Token);
            __mainWindow.ReplaceInvoiceLinesNewestFirst(detail.Items);
            __mainWindow.ApplyOrderTotals(detail.Totals);
        });
        // If the block ended before detail was assigned, the method stops here, leaving the screen
        // and print context unchanged.
        if (detail is null)
        {
            return;
        }

        // The order is stored before the identity call, so the reprint selection is set even if
        // that call fails.
        __mainWindow.selectedReprintOrder = order;
        try
        {
            __mainWindow.selectedPrintIdentity = await __mainWindow.api.GetOrderIdentityAsync(order.Id, __mainWindow.lifetime.Token);
            // The order is replaced by the value WithReceiptEmailState returns, and the rest of
            // the method uses that value.
            order = ReprintTransactionsController.WithReceiptEmailState(order, __mainWindow.selectedPrintIdentity);
            __mainWindow.selectedReprintOrder = order;
        }
        catch (Exception ex)
        {
            // A failed identity lookup is logged and does not block the detail view; printing and
            // email then go ahead without the saved identity.
            __mainWindow.selectedPrintIdentity = null;
            FileLogger.Error("Saved order identity could not be loaded for customer history printing.", ex);
        }
        // The receipt email address comes from the saved identity if it is not blank, otherwise
        // from the selected customer's email.
        __mainWindow.PrepareReceiptEmailForOrder(order.Id, MainWindow.FirstNonBlank(__mainWindow.selectedPrintIdentity?.CustomerEmail, __mainWindow.selectedCustomer?.Email));
        __mainWindow.vehicleOrderHistoryLocationName = detail.LocationName;
        __mainWindow.vehicleOrderHistoryLocationAddressLine1 = detail.LocationAddressLine1;
        __mainWindow.vehicleOrderHistoryLocationAddressLine2 = detail.LocationAddressLine2;
        __mainWindow.vehicleOrderHistoryLocationCity = detail.LocationCity;
        __mainWindow.vehicleOrderHistoryLocationState = detail.LocationState;
        __mainWindow.vehicleOrderHistoryLocationPostalCode = detail.LocationPostalCode;
        __mainWindow.vehicleOrderHistoryLocationPhone = detail.LocationPhone;
        __mainWindow.vehicleOrderHistoryPaymentMethod = detail.PaymentMethod;
        __mainWindow.vehicleOrderHistoryPaymentReference = detail.PaymentReference;
        __mainWindow.vehicleOrderHistoryClosedAt = detail.ClosedAt;
        __mainWindow.vehicleOrderHistoryReceiptNotes = detail.ReceiptNotes;
        // Null recommendation or inspection lists become empty collections, the same values
        // ClearVehicleOrderHistoryPrintContext uses.
        __mainWindow.vehicleOrderHistoryRecommendations = detail.Recommendations ?? [];
        __mainWindow.vehicleOrderHistoryCashierName = detail.CashierName;
        __mainWindow.vehicleOrderHistoryPitName = detail.PitName;
        __mainWindow.vehicleOrderHistoryInspectionResults = detail.InspectionResults ?? [];
        // Keeps the history vehicle's Id but takes names and identifiers from the order. The
        // odometer from the detail wins over the order's; for example, detail null and order
        // 45,000 gives 45,000.
        __mainWindow.selectedVehicle = new VehicleSummary(
            __mainWindow.customerVehicleHistoryVehicle.Id,
            order.Vehicle,
            order.Plate,
            order.Vin,
            order.Customer,
            detail.Odometer ?? order.Odometer);
        // Marks the loaded sale as the active, closed, non-quote order, and clears staff selection
        // and photos left over from any earlier order.
        __mainWindow.activeOrderId = order.Id;
        __mainWindow.activeOrderNumber = InvoiceIdentityPresentation.DisplayNumber(order.InvoiceNumber, order.OrderNumber);
        __mainWindow.activeOrderClosed = true;
        __mainWindow.activeOrderIsQuote = false;
        __mainWindow.activeOrderSummary = null;
        __mainWindow.orderStaffWorkflow.ClearSelection();
        __mainWindow.showOrderStaffOverlay = false;
        __mainWindow.OrderStaffMessage = "";
        __mainWindow.ClearOrderPhotos();

        __mainWindow.currentScreen = "customer-order-history-detail";
        // Both the header and the extra VOIDED card below depend on the same voided-status check.
        __mainWindow.HeaderTitle = OrderHistoryPresentation.IsVoidedOrderStatus(order.Status) ? "Voided Sale" : "Sale Details";
        __mainWindow.ScreenTitle = InvoiceIdentityPresentation.DisplayNumber(order.InvoiceNumber, order.OrderNumber);
        __mainWindow.ScreenSubtitle = ProductNavigationPolicy.CompactJoin(order.Date, order.Vehicle, order.Customer, OrderHistoryPresentation.TransactionStateLabel(order.Status, order.PaymentStatus, order.RefundedTotal, order.Total));
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = true;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        if (OrderHistoryPresentation.IsVoidedOrderStatus(order.Status))
        {
            __mainWindow.Cards.Add(__mainWindow.InfoCard(
                "customer-order-history-voided-status",
                "VOIDED",
                ProductNavigationPolicy.CompactJoin("This transaction is voided", order.VoidedAt),
                "No further adjustment",
                __mainWindow.red,
                "\uE10A"));
        }
        // Card order is fixed: the optional VOIDED card, then print, email, payment, service
        // record and team cards, then the adjustment cards.
        __mainWindow.Cards.Add(__mainWindow.MenuCard("reprint-print-invoice", "Print Invoice", __mainWindow.PrinterSelectionSubtitle("invoice", "invoice printer"), detail.Totals.Total.ToString("C"), __mainWindow.red, "\uE749"));
        __mainWindow.Cards.Add(__mainWindow.ReceiptEmailActionCard(order, "Email Order"));
        __mainWindow.Cards.Add(__mainWindow.InfoCard("customer-order-history-payment", OrderHistoryPresentation.TransactionStateLabel(order.Status, order.PaymentStatus, order.RefundedTotal, order.Total), ProductNavigationPolicy.CompactJoin(MainWindow.FirstNonBlank(detail.PaymentMethod, "Payment recorded"), detail.PaymentReference), detail.Totals.Total.ToString("C"), __mainWindow.TransactionAccent(order), "\uE8C7"));
        __mainWindow.Cards.Add(__mainWindow.InfoCard(
            "customer-order-history-record",
            "Service Record",
            ProductNavigationPolicy.CompactJoin(detail.LocationName, detail.ClosedAt, detail.Odometer is null ? "Mileage not recorded" : $"Odometer {detail.Odometer.Value:N0}"),
            "Read only",
            __mainWindow.blue,
            "\uE81C"));
        __mainWindow.Cards.Add(__mainWindow.InfoCard(
            "customer-order-history-team",
            "Order Team",
            ProductNavigationPolicy.CompactJoin(
                $"Cashier: {MainWindow.FirstNonBlank(detail.CashierName, "Not recorded")}",
                $"Pit: {MainWindow.FirstNonBlank(detail.PitName, "Not recorded")}"),
            "Read only",
            __mainWindow.slate,
            "\uE77B"));
        // Adjustment cards are added after the read-only info cards, so they appear last.
        __mainWindow.AddClosedOrderAdjustmentCards();
        __mainWindow.RefreshShell(true);
        // Photos load without being awaited. The screen is refreshed first, and photos arrive
        // afterwards.
        _ = __mainWindow.LoadOrderPhotosAsync(order.Id);
    }

    /// <summary>
    /// Resets every print-context field that the detail method fills: strings to empty and lists to
    /// empty collections, never null.
    /// </summary>
    internal static void ClearVehicleOrderHistoryPrintContext(this MainWindow __mainWindow)
    {
        __mainWindow.vehicleOrderHistoryLocationName = "";
        __mainWindow.vehicleOrderHistoryLocationAddressLine1 = "";
        __mainWindow.vehicleOrderHistoryLocationAddressLine2 = "";
        __mainWindow.vehicleOrderHistoryLocationCity = "";
        __mainWindow.vehicleOrderHistoryLocationState = "";
        __mainWindow.vehicleOrderHistoryLocationPostalCode = "";
        __mainWindow.vehicleOrderHistoryLocationPhone = "";
        __mainWindow.vehicleOrderHistoryPaymentMethod = "";
        __mainWindow.vehicleOrderHistoryPaymentReference = "";
        __mainWindow.vehicleOrderHistoryClosedAt = "";
        __mainWindow.vehicleOrderHistoryReceiptNotes = "";
        __mainWindow.vehicleOrderHistoryRecommendations = [];
        __mainWindow.vehicleOrderHistoryCashierName = "";
        __mainWindow.vehicleOrderHistoryPitName = "";
        __mainWindow.vehicleOrderHistoryInspectionResults = [];
    }
}
