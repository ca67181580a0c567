/*
 * Holds a maintenance recommendation whose display interval is derived from its own fields, and a
 * section pairing an action with raw JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelreVo;

public sealed record ManufacturerMaintenanceRecommendation(
    string Service,
    string Action,
    string Interval,
    string Qualifier,
    bool SevereService,
    string Source,
    string ItemCode,
    string ActionCode,
    int? IntervalMiles = null,
    int? IntervalMonths = null,
    string FrequencyCode = "")
{
    /// <summary>
    /// Derived from Interval, so it is kept out of JSON output.
    /// </summary>
    [JsonIgnore]
    public string ScheduleIntervalText
    {
        get
        {
            // With FrequencyCode "1" after trimming, "Every 30,000 miles" becomes "At 30,000
            // miles"; otherwise Interval is returned, or empty text when it is null.
            if (string.Equals(FrequencyCode?.Trim(), "1", System.StringComparison.Ordinal)
                && Interval is not null
                && Interval.StartsWith("Every ", System.StringComparison.Ordinal))
            {
                return "At " + Interval["Every ".Length..];
            }

            return Interval ?? "";
        }
    }
}

public sealed record VehicleServiceSnapshotSection(string Action, JsonElement Data);
