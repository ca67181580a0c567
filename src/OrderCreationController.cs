/*
 * Window extensions that create a new order and move the workflow to its next screen. The quick
 * path parses the odometer, creates an order through the API inside a busy wrapper, resets the
 * active-order fields, adds the configured shop fee and opens the quarts screen. The vehicle path
 * needs a selected vehicle, stamps the odometer on it, remembers the profile, then starts an order
 * for that vehicle and customer. A server message containing "resumed" means an existing open
 * order came back, so the fee is skipped and its detail screen is shown instead of oil selection.
 */
namespace MelreVo;

internal static class OrderCreationController
{
    internal static string NormalizeInputTextForScreen(this MainWindow __mainWindow, string value)
    {
        // Odometer screens keep digits, the quarts screen keeps a decimal, and the lookup and
        // vehicle-entry screens normalize input as a plate; any other screen passes text
        // unchanged.
        return __mainWindow.currentScreen switch
        {
            "quick-odometer" or "vehicle-odometer" => OrderInputPolicy.DigitsOnly(value),
            "quick-quarts" => OrderInputPolicy.DecimalOnly(value),
            "vehicle-lookup" or "reprint-search" or "parts-lookup" or "vehicle-vin-required" or "new-vehicle" or "obd2-lookup" or "obd2-detail" =>
                OrderInputPolicy.NormalizePlate(value),
            _ => value
        };
    }

    internal static async Task CreateQuickOrderAndContinueAsync(this MainWindow __mainWindow)
    {
        StartNewOrderController.ClearPriorOrderPrintContext(__mainWindow);
        // The input is read before the busy wrapper runs, while it still holds the typed odometer.
        var odometer = OrderInputPolicy.ParseOdometerOrZero(__mainWindow.InputText);
        await __mainWindow.WithBusyAsync("Creating quick sale", async () =>
        {
        var created = await __mainWindow.api.CreateQuickOrderAsync(odometer, __mainWindow.lifetime.Token);
        // These fields are reset together so later screens see a fresh open, non-quote order with
        // no cached summary or discount.
        __mainWindow.activeOrderId = created.OrderId;
        __mainWindow.activeOrderNumber = InvoiceIdentityPresentation.DisplayNumber(created.InvoiceNumber, created.OrderNumber);
        __mainWindow.activeOrderClosed = false;
        __mainWindow.activeOrderIsQuote = false;
        __mainWindow.SetActiveOrderOpenedAt(created.OrderId, created.OpenedAt, overwrite: true);
        __mainWindow.activeOrderSummary = null;
        __mainWindow.ClearOrderDiscount();
        await __mainWindow.AddConfiguredShopServiceFeeAsync();
        });
        __mainWindow.ShowQuickQuarts();
    }

    internal static async Task CreateVehicleOrderAndContinueAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.selectedVehicle is null)
        {
            __mainWindow.FooterRight = "Select a vehicle first";
            return;
        }
        StartNewOrderController.ClearPriorOrderPrintContext(__mainWindow);

        var odometer = OrderInputPolicy.ParseOdometerOrZero(__mainWindow.InputText);
        // The record is copied with the new odometer rather than mutated, and the same value is
        // kept as the workflow odometer.
        __mainWindow.selectedVehicle = __mainWindow.selectedVehicle with { Odometer = odometer };
        __mainWindow.workflowOdometer = odometer;
        await __mainWindow.RememberVehicleProfileAsync(__mainWindow.selectedVehicle);
        // Captured inside the busy lambda so the resumed check below can use it; it stays null if
        // the lambda never assigns it.
        OrderCreateResult? createdOrder = null;
        await __mainWindow.WithBusyAsync("Creating order", async () =>
        {
            var created = await __mainWindow.api.StartOrderAsync(
                __mainWindow.selectedVehicle.Id,
                __mainWindow.selectedCustomer?.Id > 0 ? __mainWindow.selectedCustomer.Id : null,
                odometer,
                __mainWindow.isWalkInCustomer,
                __mainWindow.selectedFleetAccount?.Id,
                __mainWindow.lifetime.Token);
            createdOrder = created;
        __mainWindow.activeOrderId = created.OrderId;
        __mainWindow.activeOrderNumber = InvoiceIdentityPresentation.DisplayNumber(created.InvoiceNumber, created.OrderNumber);
        __mainWindow.activeOrderClosed = false;
        __mainWindow.activeOrderIsQuote = false;
        __mainWindow.SetActiveOrderOpenedAt(created.OrderId, created.OpenedAt, overwrite: true);
        __mainWindow.activeOrderSummary = null;
        __mainWindow.ClearOrderDiscount();
        // A resumed order already existed, so the configured fee is added only to newly started
        // ones.
        if (!created.Message.Contains("resumed", StringComparison.OrdinalIgnoreCase))
        {
            await __mainWindow.AddConfiguredShopServiceFeeAsync();
        }
        });
        // Comparing to true also covers a null createdOrder.
        if (createdOrder?.Message.Contains("resumed", StringComparison.OrdinalIgnoreCase) == true)
        {
            // The summary for the detail screen is built locally from the selected vehicle, with
            // fixed "Bay" and "open" values, instead of being fetched.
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
                false,
                __mainWindow.selectedVehicle.Odometer,
                __mainWindow.isWalkInCustomer,
                "open",
                null,
                "",
                OpenedAt: createdOrder.OpenedAt));
            return;
        }
        // Oil specs are loaded only when no quart amount has been chosen yet and the vehicle has a
        // positive id.
        if (__mainWindow.selectedQuarts <= 0 && __mainWindow.selectedVehicle.Id > 0)
        {
            await __mainWindow.LoadSelectedVehicleOilSpecsAsync(__mainWindow.selectedVehicle.Id);
        }
        await __mainWindow.StartOilSelectionAsync();
    }
}
