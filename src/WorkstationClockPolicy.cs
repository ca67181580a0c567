/*
 * Decides whether a workstation clock is acceptable by comparing it with a server timestamp and by
 * mapping the store's IANA zone name to a Windows zone id. The result record carries the verdict,
 * the absolute difference, the expected zone and a message for the operator.
 */
using System.Globalization;

namespace MelreVo;

public sealed record WorkstationClockCheck(
    bool IsValid,
    TimeSpan Difference,
    string ExpectedTimeZone,
    string Message);

public static class WorkstationClockPolicy
{
    /// <summary>
    /// The bound is inclusive, so a difference of exactly two minutes still passes.
    /// </summary>
    public static readonly TimeSpan AllowedDifference = TimeSpan.FromMinutes(2);

    public static WorkstationClockCheck Evaluate(
        string serverLocalTime,
        string locationTimeZone,
        DateTime workstationLocalTime,
        string workstationTimeZoneId)
    {
        var expectedTimeZone = WindowsTimeZoneId(locationTimeZone);

        if (!DateTime.TryParse(
            serverLocalTime,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces,
            out var serverTime))
        {
            // An unparsable server time gets TimeSpan.MaxValue as its difference, so it is always
            // invalid and is never mistaken for a zero gap.
            return new WorkstationClockCheck(false, TimeSpan.MaxValue, expectedTimeZone,
                "SyviDex could not verify this workstation's date and time.");
        }

        var difference = (serverTime - workstationLocalTime).Duration();
        // An empty expected zone skips the zone check. Any other value must equal the workstation
        // id, ignoring case.
        var timeZoneIsValid = expectedTimeZone.Length == 0 ||
            string.Equals(expectedTimeZone, workstationTimeZoneId, StringComparison.OrdinalIgnoreCase);
        var isValid = difference <= AllowedDifference && timeZoneIsValid;

        var message = isValid
            ? "Workstation date, time, and time zone are valid."
            : $"This workstation differs from the store clock by {Math.Ceiling(difference.TotalMinutes):0} minute(s) " +
              $"or uses the wrong time zone. Expected: {expectedTimeZone}.";

        return new WorkstationClockCheck(isValid, difference, expectedTimeZone, message);
    }

    public static string WindowsTimeZoneId(string value) => (value ?? "").Trim() switch
    {
        "America/New_York" or "America/Detroit" => "Eastern Standard Time",
        "America/Chicago" => "Central Standard Time",
        "America/Denver" => "Mountain Standard Time",
        "America/Phoenix" => "US Mountain Standard Time",
        "America/Los_Angeles" => "Pacific Standard Time",
        "America/Anchorage" => "Alaskan Standard Time",
        "Pacific/Honolulu" => "Hawaiian Standard Time",
        var ianaOrWindows => ianaOrWindows
    };
}
