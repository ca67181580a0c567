/*
 * Immutable records hold report rows. Quantities show up to two decimals, and the transaction
 * amount uses the current culture's currency format.
 */
using System;
using System.Linq;
using System.Globalization;

namespace MelreVo
{
    public sealed record DrawerActivitySummary(string Time, string Outcome, string Reason, string RequestedBy, string AuthorizedBy, string Workstation);
    public sealed record ItemUsageSummary(string Item, decimal Qty, decimal Total);
    public sealed record CategoryUsageSummary(string Category, string Label, decimal Qty, decimal Total, string Unit)
    {
        /// <summary>
        /// The " qt" suffix is added only when Unit is "qt", ignoring case. "0.##" drops trailing
        /// zeros, so 2.50 shows as "2.5".
        /// </summary>
        public string QuantityText => string.Equals(Unit, "qt", StringComparison.OrdinalIgnoreCase)
            ? Qty.ToString("0.##", CultureInfo.CurrentCulture) + " qt"
            : Qty.ToString("0.##", CultureInfo.CurrentCulture);
    }
    public sealed record OilSupplyUsageSummary(string SupplyType, string Label, int Services, decimal Qty, decimal Total)
    {
        /// <summary>
        /// Always suffixed with quarts, whatever SupplyType holds.
        /// </summary>
        public string QuantityText => Qty.ToString("0.##", CultureInfo.CurrentCulture) + " qt";
    }
    /// <summary>
    /// Date defaults to empty, so rows can be built without it.
    /// </summary>
    public sealed record OrderTimelineSummary(string Time, string OrderNumber, string Vehicle, string Customer, string Status, decimal Total, string Date = "");
    public sealed record TransactionActivitySummary(string Date, string Time, string Type, decimal Amount)
    {
        /// <summary>
        /// Blank parts are skipped, so an empty Date with Time "9:00" gives "9:00" with no
        /// separator.
        /// </summary>
        public string DateTimeText => string.Join(" · ", new[] { Date, Time }.Where(value => !string.IsNullOrWhiteSpace(value)));
        public string AmountText => Amount.ToString("C");
    }
}
