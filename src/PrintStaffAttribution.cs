/*
 * Picks the cashier and pit names for a print from several optional sources, each under the same
 * precedence.
 */
using System.Linq;

namespace MelreVo;

public sealed record PrintStaffAttribution(string CashierName, string PitName);

public static class PrintStaffAttributionPolicy
{
    public static PrintStaffAttribution Resolve(
        bool historicalPrint,
        string? historicalCashier,
        string? historicalPit,
        string? vehicleHistoryCashier,
        string? vehicleHistoryPit,
        string? reprintCashier,
        string? reprintPit,
        string? liveCashier,
        string? livePit,
        string? preparedCashier,
        string? preparedPit)
    {
        // Each name is resolved on its own, so the cashier may come from the reprint source while
        // the pit comes from the live one.
        return new PrintStaffAttribution(
            ResolveName(historicalPrint, historicalCashier, vehicleHistoryCashier, reprintCashier, liveCashier, preparedCashier),
            ResolveName(historicalPrint, historicalPit, vehicleHistoryPit, reprintPit, livePit, preparedPit));
    }

    private static string ResolveName(
        bool historicalPrint,
        string? historicalName,
        string? vehicleHistoryName,
        string? reprintName,
        string? liveName,
        string? preparedName)
    {
        // A historical print tries the historical, vehicle-history and reprint names in that
        // order, and any other print tries reprint, live and prepared. The first non-blank value
        // is trimmed, and an empty string is returned when none is found. For example, with a
        // reprint name of "  " and a live name of " Pit 3 ", the result is "Pit 3".
        return (historicalPrint
            ? new[] { historicalName, vehicleHistoryName, reprintName }
            : new[] { reprintName, liveName, preparedName })
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
            ?.Trim() ?? "";
    }
}
