namespace MelreVo;

public partial class MainWindow
{
    /// <summary>
    /// A saved visit being printed: while it is set, the print helpers read the order, its sale
    /// detail and its saved identity instead of the live order.
    /// </summary>
    internal sealed record HistoricalVisitPrintContext(
        OrderSummary Order,
        VehicleOrderDetailResult Detail,
        OrderIdentitySummary Identity);

    /// <summary>
    /// Spec viscosities split into the normal-weather grade and the extreme-weather grades.
    /// </summary>
    internal sealed record OilWeatherViscosityGroups(
        IReadOnlyList<string> Normal,
        IReadOnlyList<string> Extreme);

    /// <summary>
    /// A parsed viscosity grade such as 5W-30: winter weight 5, operating weight 30.
    /// </summary>
    internal readonly record struct OilViscosityGrade(int WinterWeight, int OperatingWeight);

    /// <summary>
    /// The customer and vehicle shown side by side in a choice dialog, each value already
    /// formatted for display.
    /// </summary>
    internal sealed record DriveChoiceComparison(
        string CustomerName,
        string CustomerPhone,
        string CustomerEmail,
        string CustomerAddress,
        string VehicleName,
        string VehiclePlate,
        string VehicleVin,
        string VehicleCustomer);

    /// <summary>
    /// Collects one oil choice card (a brand, an oil type or customer-provided oil) while the
    /// products are read. Viscosities are kept once each, ignoring case, in sorted order, and a
    /// choice that ever needed manual verification keeps needing it.
    /// </summary>
    internal sealed class OilChoiceAccumulator(string kind, string value, bool requiresManualVerification)
    {
        public string Kind { get; } = kind;
        public string Value { get; } = value;
        public bool RequiresManualVerification { get; set; } = requiresManualVerification;
        public SortedSet<string> AvailableViscosities { get; } = new(StringComparer.OrdinalIgnoreCase);

        public OilChoiceOption ToOption() =>
            new(Kind, Value, AvailableViscosities.ToArray(), RequiresManualVerification);
    }

    /// <summary>
    /// Every input of the shell layout pass. Two equal keys mean the layout would come out the
    /// same, so the pass can be skipped.
    /// </summary>
    internal readonly record struct ShellLayoutRefreshKey(
        double Width,
        double Height,
        double CardItemsWidth,
        string CurrentScreen,
        bool OneScreenOrderEnabled,
        bool ShowInvoice,
        bool ShowInput,
        int CardCount,
        int RequestedCardColumns,
        bool HasInvoiceRailColumn,
        bool HasStickyOneScreenSaleColumn,
        bool HasBodyOneScreenSaleColumn);
}
