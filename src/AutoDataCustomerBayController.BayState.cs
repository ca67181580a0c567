namespace MelreVo;

internal static partial class AutoDataCustomerBayController
{
    /// <summary>
    /// Puts a saved bay back on screen; the inverse of SaveCurrentAutoDataPreviewBayState. The
    /// active order follows the bay, so a later save cannot carry the previous bay's order number
    /// into this one.
    /// </summary>
    internal static void LoadAutoDataPreviewBayState(this MainWindow window, AutoDataPreviewBayState state)
    {
        window.activeOrderId = state.OrderId > 0 ? state.OrderId : null;
        window.activeOrderNumber = state.OrderNumber;
        window.AutoDataPreviewCustomerName = state.CustomerName;
        window.AutoDataPreviewAccountNumber = state.AccountNumber;
        window.AutoDataPreviewVin = state.Vin;
        window.AutoDataPreviewStreet = state.Street;
        window.AutoDataPreviewMileage = state.Mileage;
        window.AutoDataPreviewCarId = state.CarId;
        window.AutoDataPreviewZip = state.Zip;
        window.AutoDataPreviewInspect = state.Inspect;
        window.AutoDataPreviewPlateNumber = state.PlateNumber;
        window.autoDataPreviewVehicleId = state.VehicleId;
        window.AutoDataPreviewLastOil = state.LastOil;
        window.AutoDataPreviewPhone = state.Phone;
        window.AutoDataPreviewQuantity = state.Quantity;
        window.AutoDataPreviewLastFilter = state.LastFilter;
        window.autoDataPreviewUpperTechUserId = state.UpperTechUserId;
        window.autoDataPreviewLowerTechUserId = state.LowerTechUserId;
        window.autoDataPreviewUpperTechName = state.UpperTechName;
        window.autoDataPreviewLowerTechName = state.LowerTechName;
        window.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewUpperTechDisplay));
        window.OnPropertyChanged(nameof(MainWindow.AutoDataPreviewLowerTechDisplay));
        window.autoDataPreviewDiscountMode = state.DiscountMode;
        window.autoDataPreviewCouponMode = state.CouponMode;
        window.AutoDataPreviewDiscountText = state.DiscountText;
        window.AutoDataPreviewCouponText = state.CouponText;
        // The selection is cleared before the lines, as in ResetAutoDataPreviewInvoiceLines.
        window.SelectAutoDataPreviewInvoiceLine(null);
        window.AutoDataPreviewInvoiceLines.Clear();
        foreach (var (line, index) in state.InvoiceLines.Select((line, index) => (line, index)))
            window.AutoDataPreviewInvoiceLines.Add(AutoDataPreviewLinePolicy.CopyAutoDataPreviewInvoiceLine(line, index + 1));
        AutoDataPreviewController.RefreshAutoDataPreviewAdjustmentBindings(window);
    }
}
