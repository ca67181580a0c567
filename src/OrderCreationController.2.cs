/*
 * Extension methods on the main window that filter typed input according to the current screen and
 * start a new order, either a quick sale or an order for the selected vehicle. Both creators clear
 * the prior print context, parse the odometer from the input text, and call the API inside a busy
 * wrapper. They then reset the window's active-order fields (id, display number, closed and quote
 * flags, opened time, summary, discount) before moving to the next screen. The vehicle path also
 * handles a resumed order, which it detects by the word resumed in the result message.
 */
using System.Windows;

namespace MelreVo;

internal static class OrderCreationController
{
    internal static string NormalizeInputTextForScreen(this MainWindow __mainWindow, string value)
    {
        // The screen name selects the filter, and unknown screens return the text unchanged;
        // lookup-style screens share plate normalization, so " vin-1x" becomes "VIN-1X".
        return __mainWindow.currentScreen switch
        {
            "quick-odometer" or "vehicle-odometer" => OrderInputPolicy.DigitsOnly(value),
            "quick-quarts" => OrderInputPolicy.DecimalOnly(value),
            "vehicle-lookup" or
            "reprint-search" or
            "parts-lookup" or
            "vehicle-vin-required" or
            "new-vehicle" or
            "obd2-lookup" or
            "obd2-detail" => OrderInputPolicy.NormalizePlate(value),
            _ => value
        };
    }

    internal static async Task CreateQuickOrderAndContinueAsync(this MainWindow __mainWindow)
    {
        __mainWindow.ClearPriorOrderPrintContext();
        // Blank or non-numeric input gives an odometer of 0 instead of an error.
        var odo = OrderInputPolicy.ParseOdometerOrZero(__mainWindow.InputText);
        await __mainWindow.WithBusyAsync("Creating quick sale", async () =>
        {
            var quickOrder = await __mainWindow.api.CreateQuickOrderAsync(odo, __mainWindow.lifetime.Token);
            __mainWindow.activeOrderId = quickOrder.OrderId;
            __mainWindow.activeOrderNumber = InvoiceIdentityPresentation.DisplayNumber(quickOrder.InvoiceNumber, quickOrder.OrderNumber);
            __mainWindow.activeOrderClosed = false;
            __mainWindow.activeOrderIsQuote = false;
            __mainWindow.SetActiveOrderOpenedAt(quickOrder.OrderId, quickOrder.OpenedAt, parseLocalFallback: true);
            __mainWindow.activeOrderSummary = null;
            __mainWindow.ClearOrderDiscount();
            await __mainWindow.AddConfiguredShopServiceFeeAsync();
        });
        // Reached only after the busy scope has completed.
        __mainWindow.ShowQuickQuarts();
    }

    internal static async Task CreateVehicleOrderAndContinueAsync(this MainWindow __mainWindow)
    {
        // Without a selected vehicle no order is created, and the footer shows a prompt instead.
        if (__mainWindow.selectedVehicle == null)
        {
            __mainWindow.FooterRight = "Select a vehicle first";
            return;
        }

        __mainWindow.ClearPriorOrderPrintContext();
        var odo = OrderInputPolicy.ParseOdometerOrZero(__mainWindow.InputText);

        // The parsed odometer is written into a copy of the selected vehicle and into the workflow
        // field, and the profile is remembered before the order call, so it is stored even if
        // order creation then fails.
        __mainWindow.selectedVehicle = __mainWindow.selectedVehicle with { Odometer = odo };
        __mainWindow.workflowOdometer = odo;
        await __mainWindow.RememberVehicleProfileAsync(__mainWindow.selectedVehicle);

        // Declared outside the lambda so the resumed check below can read the result; it stays
        // null if the lambda never reaches the assignment.
        OrderCreateResult? createdOrder = null;
        await __mainWindow.WithBusyAsync("Creating order", async () =>
        {
            // Only a customer with a positive id is sent; a customer with id 0, or no customer at
            // all, is sent as null.
            var customerId = __mainWindow.selectedCustomer is { Id: > 0 } customer ? customer.Id : (int?)null;
            createdOrder = await __mainWindow.api.StartOrderAsync(__mainWindow.selectedVehicle.Id, customerId, odo, __mainWindow.isWalkInCustomer, __mainWindow.selectedFleetAccount?.Id, __mainWindow.lifetime.Token);
            __mainWindow.activeOrderId = createdOrder.OrderId;
            __mainWindow.activeOrderNumber = InvoiceIdentityPresentation.DisplayNumber(createdOrder.InvoiceNumber, createdOrder.OrderNumber);
            __mainWindow.activeOrderClosed = false;
            __mainWindow.activeOrderIsQuote = false;
            __mainWindow.SetActiveOrderOpenedAt(createdOrder.OrderId, createdOrder.OpenedAt, parseLocalFallback: true);
            __mainWindow.activeOrderSummary = null;
            __mainWindow.ClearOrderDiscount();
            // A resumed result does not get the shop service fee again; only results without the
            // word resumed add it.
            if (!createdOrder.Message.Contains("resumed", StringComparison.OrdinalIgnoreCase))
            {
                await __mainWindow.AddConfiguredShopServiceFeeAsync();
            }
        });

        // A resumed order goes straight to its detail view and skips oil selection. The summary is
        // built from the create result and the selected vehicle, with fixed values for bay, status
        // and identity.
        if (createdOrder != null && createdOrder.Message.Contains("resumed", StringComparison.OrdinalIgnoreCase))
        {
            await __mainWindow.ShowOrderDetailAsync(new OpenOrderSummary(
                createdOrder.OrderId,
                createdOrder.OrderNumber,
                __mainWindow.selectedVehicle.DisplayName,
                __mainWindow.selectedVehicle.CustomerName,
                "Bay",
                createdOrder.Total,
                __mainWindow.selectedVehicle.Id,
                __mainWindow.selectedVehicle.Plate,
                __mainWindow.selectedVehicle.Vin,
                AcesPending: false,
                Odometer: __mainWindow.selectedVehicle.Odometer,
                IsWalkIn: __mainWindow.isWalkInCustomer,
                OrderStatus: "open",
                BayId: null,
                BayName: "",
                Identity: null,
                OpenedAt: createdOrder.OpenedAt,
                ShopDisplayName: ""));
            return;
        }

        // Oil specs are fetched only when no quart count has been chosen yet and the vehicle has a
        // positive id.
        if (__mainWindow.selectedQuarts <= 0 && __mainWindow.selectedVehicle.Id > 0)
        {
            await __mainWindow.LoadSelectedVehicleOilSpecsAsync(__mainWindow.selectedVehicle.Id);
        }

        await __mainWindow.StartOilSelectionAsync();
    }
}
